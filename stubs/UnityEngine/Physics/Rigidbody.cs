// Stand-in for the game engine: Rigidbody, which holds what is set on it (the project moves its bodies itself).
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }
}
