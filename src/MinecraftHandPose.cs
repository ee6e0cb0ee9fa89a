/*
 * Builds the matrix that places a held item at a given attack progress. Sine curves of the
 * progress and of its square root shift and turn the item, then fixed offsets, a model offset with
 * a Y flip and a final Z flip are chained into one matrix.
 */
using UnityEngine;
using SchoolMinecraft;

public static class MinecraftHandPose
{
    static Matrix4x4 Translate(float x, float y, float z)
    {
        return Matrix4x4.Translate(new Vector3(x, y, z));
    }

    static Matrix4x4 Rotate(float degrees, Vector3 axis)
    {
        Quaternion q = Quaternion.AngleAxis(degrees, axis);
        return Matrix4x4.Rotate(q);
    }


    public static Matrix4x4 Evaluate(float attack)
    {
        // The square root pushes the swing earlier: attack 0.25 gives af 0.5, so af times PI is
        // PI/2.
        float af = Mathf.Sqrt(attack);
        float f = -0.3f * MinecraftPhysics.Sin(af * Mathf.PI);
        float f1 = 0.4f * MinecraftPhysics.Sin(af * (float)Mathf.PI * 2.0F);
        float f2 = -0.4f * MinecraftPhysics.Sin(attack * (float)Mathf.PI);
        Matrix4x4 m1 =
        Translate(f + 0.64000005f, f1 - 0.6f, f2 - 0.71999997f) *
        Rotate(45, Vector3.up) *
        Rotate(MinecraftPhysics.Sin(af * (float)Mathf.PI) * 70f, Vector3.up) *
        Rotate(MinecraftPhysics.Sin(attack * attack * (float)Mathf.PI) * -20f, Vector3.forward) *
        Translate(-1f, 3.6f, 3.5f) *
        Rotate(120f, Vector3.forward) *
        Rotate(200f, Vector3.right) *
        Rotate(-135f, Vector3.up) *
        Translate(5.6f, 0f, 0f) *
        Translate(-0.3125f, 0.125f, 0f) *
        Rotate(5.729578f, Vector3.forward);
        // setDefaultModelTransform:
        Matrix4x4 m2 = Translate(-0.0625f, -0.125f, 0f) * Matrix4x4.Scale(new Vector3(1, -1, 1));
        // Order: rot → model (item transforms go between rot and model)
        // NEGZ mirrors the final left-hand model pose back into Unity's
        // right-handed item space.
        Matrix4x4 NEGZ = Matrix4x4.Scale(new Vector3(1, 1, -1));
        // Unity applies a matrix product to a point from right to left, so m2 acts first, then m1
        // from its last factor outward, and NEGZ last.
        return
        NEGZ * m1 *
        m2;
    }
}
