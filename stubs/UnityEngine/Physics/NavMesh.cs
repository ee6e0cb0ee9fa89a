// Stand-in for the game engine: UnityEngine.AI. The whole floor counts as nav mesh; paths run straight to their end.
using System;

namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// Unlike Unity, which returns false when no nav mesh lies within maxDistance, this stub
        /// always succeeds: the hit is the source point itself, and maxDistance and the area mask
        /// are ignored.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, hit = true };
            return true;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
            => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
            => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public class NavMeshAgent : Behaviour
    {
        bool placed;
        Vector3 target;
        Vector3 simulated;
        bool updatePositionFlag = true;
        readonly float[] areaCosts = CreateAreaCosts();

        public float speed { get; set; } = 3.5f;
        public float baseOffset { get; set; }
        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
        public bool hasPath { get; private set; }
        /// <summary>
        /// Always false here, so a new destination is never pending; in Unity the path can still be
        /// computing for a frame after SetDestination.
        /// </summary>
        public bool pathPending => false;
        public Vector3 destination { get => target; set => SetDestination(value); }

        // The agent stands on the nav mesh whenever it is enabled on an active object.
        public bool isOnNavMesh => isActiveAndEnabled;

        public bool updatePosition
        {
            get => updatePositionFlag;
            set
            {
                // Handing the transform back to the agent moves it to where the agent is.
                if (value && !updatePositionFlag && placed) transform.position = simulated;
                updatePositionFlag = value;
            }
        }

        Vector3 Position
        {
            get
            {
                if (!placed || updatePositionFlag) { simulated = transform.position; placed = true; }
                return simulated;
            }
        }

        static float[] CreateAreaCosts()
        {
            float[] costs = new float[32];
            for (int i = 0; i < costs.Length; i++) costs[i] = 1f;
            return costs;
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            this.target = target;
            hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
        }

        /// <summary>
        /// Always true in this stub, even off the nav mesh, where Unity's Warp returns false.
        /// </summary>
        public bool Warp(Vector3 newPosition)
        {
            simulated = newPosition;
            placed = true;
            transform.position = newPosition;
            ResetPath();
            return true;
        }

        public float GetAreaCost(int areaIndex) => areaCosts[areaIndex];
        public void SetAreaCost(int areaIndex, float areaCost) => areaCosts[areaIndex] = areaCost;

        // Moves straight toward the destination at the agent's speed.
        void Update()
        {
            Vector3 position = Position;
            if (!hasPath || isStopped) { velocity = Vector3.zero; return; }
            Vector3 toTarget = destination - position;
            float distance = toTarget.magnitude;
            float step = speed * Time.deltaTime;
            if (distance <= step)
            {
                position = destination;
                velocity = Vector3.zero;
                hasPath = false;
            }
            else
            {
                Vector3 direction = toTarget / distance;
                position += direction * step;
                velocity = direction * speed;
                Vector3 flat = new Vector3(direction.x, 0f, direction.z);
                if (flat.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(flat);
            }
            simulated = position;
            if (updatePositionFlag) transform.position = position;
        }
    }

    public enum NavMeshObstacleShape
    {
        Capsule = 0,
        Box = 1
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Capsule;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
    }

    public class NavMeshData : Object
    {
    }
}
