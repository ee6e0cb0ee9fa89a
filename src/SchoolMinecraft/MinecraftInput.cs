/*
 * One tick's controls: movement keys, jump, sneak, sprint, and yaw and pitch in degrees.
 */
using System;
using UnityEngine;

namespace SchoolMinecraft
{
    [Serializable]
    public struct MinecraftInput
    {
        public bool forward, backward, left, right, jump, sneak, sprint;
        public float yaw, pitch;
    }
}
