/*
 * Keeps player options (mouse sensitivity, field of view and a fixed table of named key bindings)
 * in static state that is loaded lazily from PlayerPrefs and written back on each effective
 * change, raising Changed afterwards. The accessors call Ensure, which reads the stored values
 * once, clamps or replaces invalid ones and fills the id lookup before any query uses it. Input
 * queries resolve an action id to its bound key and treat unknown or unbound ids as not pressed.
 * The second type is an oriented box for collision: it tests overlap with axis-aligned boxes on
 * separating axes, clips movement along one world axis and sweeps a box for the camera.
 */
using UnityEngine;
using DVec = SchoolMinecraft.DVec;
using DBox = SchoolMinecraft.DBox;
public static class MinecraftOptions {
    /// <summary>
    /// One rebindable action; reading Key goes through Ensure so a stored override has replaced the
    /// default before it is seen.
    /// </summary>
    public sealed class Binding {
        public readonly string id, label, category;
        public readonly KeyCode defaultKey;
        internal KeyCode key;
        public KeyCode Key { get { Ensure(); return key; } }
        public bool IsDefault => Key == defaultKey;
        /// <summary>
        /// key starts equal to defaultKey and only Ensure or SetBinding change it afterwards.
        /// </summary>
        internal Binding(string id, string label, string category, KeyCode key) { this.id=id; this.label=label; this.category=category; this.defaultKey=this.key=key; }
    }
    /// <summary>
    /// Bindings exposes this order and ResetBindings walks it; ids must be distinct because byId
    /// keeps only the last binding per id.
    /// </summary>
    static readonly Binding[] bindings = {
        new Binding("attack","Attack/Destroy","Gameplay",KeyCode.Mouse0),
        new Binding("pick","Pick Block","Gameplay",KeyCode.Mouse2),
        new Binding("use","Use Item/Place Block","Gameplay",KeyCode.Mouse1),
        new Binding("forward","Walk Forwards","Movement",KeyCode.W), new Binding("left","Strafe Left","Movement",KeyCode.A),
        new Binding("back","Walk Backwards","Movement",KeyCode.S), new Binding("right","Strafe Right","Movement",KeyCode.D),
        new Binding("jump","Jump","Movement",KeyCode.Space), new Binding("sneak","Sneak/Dismount","Movement",KeyCode.LeftShift),
        new Binding("sprint","Sprint","Movement",KeyCode.LeftControl),
        new Binding("drop","Drop Selected Item","Inventory",KeyCode.Q), new Binding("inventory","Open/Close Inventory","Inventory",KeyCode.E),
        new Binding("swap_offhand","Swap Item With Off Hand","Inventory",KeyCode.F),
        new Binding("hotbar_1","Hotbar Slot 1","Inventory",KeyCode.Alpha1), new Binding("hotbar_2","Hotbar Slot 2","Inventory",KeyCode.Alpha2),
        new Binding("hotbar_3","Hotbar Slot 3","Inventory",KeyCode.Alpha3), new Binding("hotbar_4","Hotbar Slot 4","Inventory",KeyCode.Alpha4),
        new Binding("hotbar_5","Hotbar Slot 5","Inventory",KeyCode.Alpha5), new Binding("hotbar_6","Hotbar Slot 6","Inventory",KeyCode.Alpha6),
        new Binding("hotbar_7","Hotbar Slot 7","Inventory",KeyCode.Alpha7), new Binding("hotbar_8","Hotbar Slot 8","Inventory",KeyCode.Alpha8),
        new Binding("hotbar_9","Hotbar Slot 9","Inventory",KeyCode.Alpha9),
        new Binding("chat","Open Chat","Multiplayer",KeyCode.T), new Binding("command","Open Command","Multiplayer",KeyCode.Slash),
        new Binding("perspective","Toggle Perspective","Miscellaneous",KeyCode.F5), new Binding("fullscreen","Toggle Fullscreen","Miscellaneous",KeyCode.F11),
        new Binding("save_toolbar","Save Hotbar Activator","Creative Mode",KeyCode.C), new Binding("load_toolbar","Load Hotbar Activator","Creative Mode",KeyCode.X)
    };
    static readonly System.Collections.Generic.Dictionary<string, Binding> byId = new System.Collections.Generic.Dictionary<string, Binding>();
    /// <summary>
    /// loaded guards the one-time read in Ensure; the initial values match the fallbacks Ensure
    /// uses.
    /// </summary>
    const string Prefix = "Minecraft.Options."; static bool loaded; static float sensitivity = .5f, fieldOfView = 70f;
    public static event System.Action Changed;
    public static System.Collections.Generic.IReadOnlyList<Binding> Bindings { get { Ensure(); return bindings; } }
    public static float Sensitivity { get { Ensure(); return sensitivity; } set {
        // Clamp01 lets NaN through, so NaN is rejected after clamping; near-equal values skip the
        // write and the Changed event.
        Ensure(); value = Mathf.Clamp01(value); if (float.IsNaN(value) || Mathf.Approximately(value, sensitivity)) return;
        sensitivity = value; PlayerPrefs.SetFloat(Prefix + "Sensitivity", value); Changed?.Invoke();
    } }

    public static float FieldOfView { get { Ensure(); return fieldOfView; } set {
        // Stored and assigned values are kept within 30 to 110 degrees.
        Ensure(); value = Mathf.Clamp(value, 30f, 110f);
        if (float.IsNaN(value) || Mathf.Approximately(value, fieldOfView)) return;
        fieldOfView = value; PlayerPrefs.SetFloat(Prefix + "FieldOfView", value); Changed?.Invoke();
    } }

    /// <summary>
    /// Cubic curve over a shifted sensitivity: 0.5 gives f = 0.5 and 0.125 * 16 = 2; 0 gives 0.128;
    /// 1 gives 8.192.
    /// </summary>
    public static float LookSensitivity { get { float f = Sensitivity * .6f + .2f; return f * f * f * 8f * 2f; } }

    static void Ensure() {
        // The flag is set first, so the load runs exactly once per session.
        if (loaded) return; loaded = true;
        sensitivity = Mathf.Clamp01(PlayerPrefs.GetFloat(Prefix + "Sensitivity", .5f));
        fieldOfView = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "FieldOfView", 70f), 30f, 110f);
        // A NaN stored value survives clamping, so it is reset to the default here.
        if (float.IsNaN(sensitivity)) sensitivity = .5f;
        if (float.IsNaN(fieldOfView)) fieldOfView = 70f;
        // A stored int that is not a defined KeyCode falls back to the default key rather than
        // binding an invalid code.
        foreach(Binding b in bindings){ byId[b.id]=b; int k=PlayerPrefs.GetInt(Prefix+"Key."+b.id,(int)b.defaultKey); b.key=System.Enum.IsDefined(typeof(KeyCode),k)?(KeyCode)k:b.defaultKey; }
    }
    /// <summary>
    /// Unknown ids give KeyCode.None, which the input helpers read as not pressed.
    /// </summary>
    public static KeyCode GetBinding(string id) { Ensure(); return byId.TryGetValue(id, out Binding b) ? b.key : KeyCode.None; }
    public static void SetBinding(string id, KeyCode key) {
        Ensure(); if(!byId.TryGetValue(id,out Binding b)) throw new System.ArgumentException("Unknown Minecraft binding '"+id+"'");
        // The key is persisted as an int but not flushed to disk; Save does that. Setting the same
        // key again raises no event.
        if(!System.Enum.IsDefined(typeof(KeyCode),key)) throw new System.ArgumentOutOfRangeException("key"); if(b.key==key)return; b.key=key; PlayerPrefs.SetInt(Prefix+"Key."+id,(int)key); Changed?.Invoke();
    }
    /// <summary>
    /// Unknown ids are ignored here, whereas SetBinding throws for them.
    /// </summary>
    public static void ResetBinding(string id) { Ensure(); if(byId.TryGetValue(id,out Binding b)) SetBinding(id,b.defaultKey); }
    /// <summary>
    /// Changed fires once for each binding that actually differed from its default.
    /// </summary>
    public static void ResetBindings() { Ensure(); foreach(Binding b in bindings) SetBinding(b.id,b.defaultKey); Save(); }
    /// <summary>
    /// Resets go through the property setters and SetBinding, so each changed value is persisted
    /// and announces itself.
    /// </summary>
    public static void ResetAll() { Sensitivity=.5f; FieldOfView=70f; MinecraftControlOptions.Reset(); MinecraftVideoOptions.Reset(); MinecraftSoundOptions.Reset(); ResetBindings(); Save(); }

    public static bool HasConflict(string id) {
        // An unbound action never conflicts; any other binding sharing the key counts, regardless
        // of category.
        Ensure(); KeyCode k=GetBinding(id); if(k==KeyCode.None)return false;
        foreach(Binding b in bindings)if(b.id!=id&&b.key==k)return true; return false;
    }
    public static void Save() { PlayerPrefs.Save(); }

    public static bool GetKey(string id) => GetBinding(id) is var key && key != KeyCode.None && Input.GetKey(key);
    public static bool GetKeyDown(string id) => GetBinding(id) is var key && key != KeyCode.None && Input.GetKeyDown(key);
    public static bool GetKeyUp(string id) => GetBinding(id) is var key && key != KeyCode.None && Input.GetKeyUp(key);
    /// <summary>
    /// Maps a key to a zero-based slot: with defaults, Alpha3 matches hotbar_3 and returns 2;
    /// unmatched or None keys return -1.
    /// </summary>
    public static int HotbarIndex(KeyCode key) {
        if(key==KeyCode.None)return -1; for(int i=0;i<9;i++)if(GetBinding("hotbar_"+(i+1))==key)return i; return -1;
    }
    public static bool MatchesKey(string id, KeyCode key) => key != KeyCode.None && GetBinding(id) == key;

    public static string KeyName(KeyCode key) {
        if (key == KeyCode.None) return "Not Bound";
        // Alpha0 has the value 48, so subtracting 48 yields the digit itself.
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return ((int)key - 48).ToString();
        if (key >= KeyCode.A && key <= KeyCode.Z) return key.ToString();
        // Extra mouse buttons are numbered from one: Mouse3 gives "Button 4".
        if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) {
            int number = key - KeyCode.Mouse0;
            if (number == 0) return "Left Button";
            if (number == 1) return "Right Button";
            if (number == 2) return "Middle Button";
            return "Button " + (number + 1);
        }
        switch (key) {
            case KeyCode.LeftShift: return "Left Shift"; case KeyCode.RightShift: return "Right Shift";
            case KeyCode.LeftControl: return "Left Control"; case KeyCode.RightControl: return "Right Control";
            case KeyCode.LeftAlt: return "Left Alt"; case KeyCode.RightAlt: return "Right Alt";
            case KeyCode.Return: return "Enter"; case KeyCode.KeypadEnter: return "Keypad Enter";
            case KeyCode.UpArrow: return "Up Arrow"; case KeyCode.DownArrow: return "Down Arrow";
            case KeyCode.LeftArrow: return "Left Arrow"; case KeyCode.RightArrow: return "Right Arrow";
            case KeyCode.Slash: return "/"; case KeyCode.Backslash: return "\\"; case KeyCode.BackQuote: return "`";
            case KeyCode.Minus: return "-"; case KeyCode.Equals: return "="; case KeyCode.LeftBracket: return "[";
            case KeyCode.RightBracket: return "]"; case KeyCode.Semicolon: return ";"; case KeyCode.Quote: return "'";
            case KeyCode.Comma: return ","; case KeyCode.Period: return ".";
            // Keys without a friendly name fall back to the enum name.
            default: return key.ToString(); }
    }
}
/// <summary>
/// Box with arbitrary orientation, given by a center, half extents and three basis vectors, tested
/// against axis-aligned boxes.
/// </summary>
public sealed class MinecraftOrientedShape : SchoolMinecraft.IMinecraftDetailedShape {
    /// <summary>
    /// Candidate separating axes: three world axes, three box axes and up to nine cross products,
    /// at most fifteen in all.
    /// </summary>
    readonly DVec center, half; readonly DVec[] basis; readonly System.Collections.Generic.List<DVec> axes=new System.Collections.Generic.List<DVec>();
    /// <summary>
    /// Cross products of nearly parallel axes are dropped since they give no direction; the rest
    /// are normalised so projections compare as distances.
    /// </summary>
    public MinecraftOrientedShape(DVec center, DVec half, DVec x, DVec y, DVec z){ this.center=center; this.half=half; basis=new[]{x,y,z}; DVec[] u={new DVec(1,0,0),new DVec(0,1,0),new DVec(0,0,1)}; axes.AddRange(u); axes.AddRange(basis); foreach(DVec a in u)foreach(DVec b in basis){ DVec c=new DVec(a.y*b.z-a.z*b.y,a.z*b.x-a.x*b.z,a.x*b.y-a.y*b.x); if(c.LengthSquared>1e-16)axes.Add(c*(1/System.Math.Sqrt(c.LengthSquared))); } }
    static double Dot(DVec a,DVec b)=>a.x*b.x+a.y*b.y+a.z*b.z;
    /// <summary>
    /// Sum of both boxes' projected half widths on the axis; the boxes overlap on that axis when
    /// their center distance is below this sum.
    /// </summary>
    double Radius(DVec axis,DVec boxHalf)=>System.Math.Abs(axis.x)*boxHalf.x+System.Math.Abs(axis.y)*boxHalf.y+System.Math.Abs(axis.z)*boxHalf.z+System.Math.Abs(Dot(axis,basis[0]))*half.x+System.Math.Abs(Dot(axis,basis[1]))*half.y+System.Math.Abs(Dot(axis,basis[2]))*half.z;
    /// <summary>
    /// Separated as soon as any axis shows a gap; touching within 1e-7 also counts as separated.
    /// </summary>
    public bool Intersects(DBox box){ DVec d=(box.min+box.max)*.5-center,h=(box.max-box.min)*.5; foreach(DVec a in axes)if(System.Math.Abs(Dot(d,a))>=Radius(a,h)-1e-7)return false; return true; }
    /// <summary>
    /// For each axis it solves the fraction t of the move where projections overlap and intersects
    /// these ranges. Moves with no contact, contact beyond the move or an overlap already present
    /// at the start are returned whole; otherwise the move shrinks to first contact, for example lo
    /// = 0.25 with amount 2 gives 0.5.
    /// </summary>
    public double ClipAxis(DBox box,int direction,double amount){ DVec d=(box.min+box.max)*.5-center,h=(box.max-box.min)*.5; double lo=double.NegativeInfinity,hi=double.PositiveInfinity; foreach(DVec axis in axes){ double p=Dot(d,axis),r=Radius(axis,h),v=axis.Get(direction)*amount; if(System.Math.Abs(v)<1e-12){ if(System.Math.Abs(p)>=r-1e-7)return amount; continue; } double t0=(-r-p)/v,t1=(r-p)/v; if(t0>t1){double t=t0;t0=t1;t1=t;} lo=System.Math.Max(lo,t0);hi=System.Math.Min(hi,t1); if(lo>hi)return amount; } return (lo<-1e-7||lo>1||hi<0)?amount:amount*System.Math.Max(0,lo); }
    // Returns how far along the movement the box first hits this shape.
    public double CameraSweepFraction(DBox box,DVec movement){ DVec d=(box.min+box.max)*.5-center,h=(box.max-box.min)*.5; double lo=double.NegativeInfinity,hi=double.PositiveInfinity; foreach(DVec axis in axes){ double p=Dot(d,axis),r=Radius(axis,h),v=Dot(movement,axis); if(System.Math.Abs(v)<1e-12){ if(System.Math.Abs(p)>=r-1e-7)return 1; continue; } double t0=(-r-p)/v,t1=(r-p)/v; if(t0>t1){double t=t0;t0=t1;t1=t;} lo=System.Math.Max(lo,t0);hi=System.Math.Min(hi,t1); if(lo>hi)return 1; } if(hi<0||lo>1)return 1; if(lo<0)return Intersects(box.Move(movement))?0:1; return System.Math.Max(0,lo); }
    /// <summary>
    /// Adds the heights of all eight corners; bits 0, 1 and 2 of i choose the sign along each basis
    /// axis, so i = 5 takes +x, -y, +z.
    /// </summary>
    public void GetStepCoordinates(System.Collections.Generic.List<double> coordinates){ for(int i=0;i<8;i++)coordinates.Add(center.y+basis[0].y*half.x*((i&1)==0?-1:1)+basis[1].y*half.y*((i&2)==0?-1:1)+basis[2].y*half.z*((i&4)==0?-1:1)); }
}
