/*
 * Interfaces and enums the physics step uses to query the world: boxes near a region, shapes with
 * their own clipping and step heights, and an optional check that clears fall distance.
 */
using System.Collections.Generic;

namespace SchoolMinecraft
{
    public enum FluidKind { None, Water, Lava }

    public interface IMinecraftCollisionWorld
    {
        void GetShapes(DBox region, List<DBox> shapes);
    }

    public interface IMinecraftDetailedShape
    {
        bool Intersects(DBox box);
        double ClipAxis(DBox box, int axis, double amount);
        void GetStepCoordinates(List<double> coordinates);
    }

    public interface IMinecraftFallResetWorld
    {
        bool ResetsFallDistance(DVec start, DVec movement);
    }

    public enum PlayerPose { Standing, Crouching, Swimming, FallFlying }
}
