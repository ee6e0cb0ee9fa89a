using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Holds the school's navmesh data and reports whether it is currently
/// available to the Minecraft session.
/// </summary>
[DefaultExecutionOrder(-3000)]
[DisallowMultipleComponent]
public sealed class MinecraftSchoolNavigationData:MonoBehaviour
{
    public NavMeshData navigation;

    /// <summary>
    /// Only the last enabled instance holding data is current; one disabled later clears it without
    /// falling back to another.
    /// </summary>
    static MinecraftSchoolNavigationData current;

    public static bool IsAvailable
    {
        get{return current!=null&&current.isActiveAndEnabled&&current.navigation!=null;}
    }

    void OnEnable()
    {
        if(navigation!=null)current=this;
    }

    void OnDisable()
    {
        if(current==this)current=null;
    }
}
