// Stand-in for the Unity engine (not Unity's code): a plain navigation mesh, the plane y = 0, with
// straight paths on it, and agents that walk them.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public Vector3[] corners => (Vector3[])points.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        private static Vector3 OnPlane(Vector3 point) => new Vector3(point.x, 0f, point.z);

        /// <summary>Succeeds when the point is within maxDistance of the plane.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = OnPlane(sourcePosition) };
            // Only the height is tested against maxDistance and areaMask is ignored, whereas Unity
            // finds the nearest point on the baked mesh within that radius.
            return Mathf.Abs(sourcePosition.y) <= maxDistance;
        }

        /// <summary>The straight path [start, end] on the plane.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.points = new[] { OnPlane(sourcePosition), OnPlane(targetPosition) };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        private Vector3[] corners;
        private int nextCorner;
        public float speed { get; set; } = 3.5f;
        /// <summary>
        /// Acceleration, angularSpeed, autoBraking and stoppingDistance are stored but never read
        /// by Advance, which moves at full speed and snaps the rotation, unlike Unity's agent,
        /// whose motion they shape.
        /// </summary>
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public bool autoBraking { get; set; } = true;
        public float stoppingDistance { get; set; }
        public bool updateRotation { get; set; } = true;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; private set; }
        /// <summary>
        /// Always false here, whereas in Unity it is true while a requested path is still being
        /// computed.
        /// </summary>
        public bool pathPending => false;
        public bool hasPath => corners != null;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public bool isOnNavMesh => enabled && Mathf.Abs(transform.position.y) < 0.1f;

        public float remainingDistance
        {
            get
            {
                if (corners == null) return 0f;
                float total = Vector3.Distance(transform.position, corners[nextCorner]);
                for (int i = nextCorner + 1; i < corners.Length; i++) total += Vector3.Distance(corners[i - 1], corners[i]);
                return total;
            }
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) =>
            NavMesh.CalculatePath(transform.position, targetPosition, areaMask, path);

        public bool SetDestination(Vector3 target)
        {
            NavMeshPath path = new NavMeshPath();
            return CalculatePath(target, path) && SetPath(path);
        }

        public bool SetPath(NavMeshPath path)
        {
            if (path.points.Length < 2) return false;
            corners = path.corners;
            nextCorner = 1;
            return true;
        }

        public void ResetPath()
        {
            corners = null;
            velocity = Vector3.zero;
        }

        /// <summary>Moves toward the next corner at speed; at the last corner the path is dropped.</summary>
        internal void Advance(float deltaTime)
        {
            velocity = Vector3.zero;
            if (!enabled || corners == null || isStopped || deltaTime <= 0f) return;
            float step = speed * deltaTime;
            Vector3 start = transform.position;
            while (corners != null && step > 0f)
            {
                Vector3 toCorner = corners[nextCorner] - transform.position;
                float distance = toCorner.magnitude;
                if (distance > step)
                {
                    transform.position += toCorner / distance * step;
                    break;
                }
                transform.position = corners[nextCorner];
                step -= distance;
                if (++nextCorner >= corners.Length) corners = null;
            }
            Vector3 moved = transform.position - start;
            if (corners != null) velocity = moved / deltaTime;
            Vector3 flat = Vector3.ProjectOnPlane(moved, Vector3.up);
            if (updateRotation && flat.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }
}
