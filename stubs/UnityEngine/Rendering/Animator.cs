// Stand-in for the game engine: Animator, known by its type only (the project looks for it among an object's parents).
namespace UnityEngine
{
    public sealed class Animator : Behaviour { }
}
