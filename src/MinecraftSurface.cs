/*
 * Per-object surface settings; Range limits all four values to 0–1 in the Inspector.
 */
using UnityEngine;

public class MinecraftSurface : MonoBehaviour
{
    [Range(0, 1)] public float bounce, friction = .6f, speedFactor = 1, jumpFactor = 1;
    [Min(0)] public float landingDamageMultiplier = 1;
}
