/*
 * Tags an object with its source mesh collider and kind label.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class MinecraftSchoolBackface : MonoBehaviour
{
    public MeshCollider source;
    public string sourceKind;
}
