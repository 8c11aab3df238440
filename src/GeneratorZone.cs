/*
 * Tracks an alarm window for a room around a generator and answers geometry queries about whether
 * points and navigation paths lie inside it. The player is looked up once in Awake. Raising a
 * threat sets an expiry time and passes the player's position and that expiry to the guard squad,
 * while ExtendAlarm can only move the expiry later. Contains tests a box centred on the zone's
 * transform plus, when a generator is set, a horizontal radius around it. ClampPosition pulls
 * points back inside slightly tighter bounds.
 */
using UnityEngine;

/// <summary>
/// A room containing an enemy generator and its resident guards.
///
/// The zone allows those guards to defend their own room.
/// </summary>
[DisallowMultipleComponent]
public class GeneratorZone : MonoBehaviour
{
    /// <summary>
    /// Full extents: x and z are centred on the transform, and y is measured upward from the
    /// transform.
    /// </summary>
    [SerializeField] private Vector3 roomSize = new Vector3(24f, 8f, 12f);
    [SerializeField, Min(1f)] private float maximumDistanceFromGenerator = 22f;
    [SerializeField] private GeneratorHealth generator;
    [SerializeField] private SoldierSquad guards;
    [SerializeField, Min(1f)] private float alarmDuration = 15f;

    private PlayerHealth player;
    /// <summary>
    /// Negative infinity makes the zone start un-alerted, because Time.time &lt; alertUntil is then
    /// false.
    /// </summary>
    private float alertUntil = float.NegativeInfinity;

    /// <summary>
    /// The alert ends when the time passes alertUntil, when the player dies, or when no player was
    /// found.
    /// </summary>
    public bool IsAlerted => player != null
                          && !player.IsDead
                          && Time.time < alertUntil;

    /// <summary>
    /// Falls back to the zone's own position when no player was found.
    /// </summary>
    public Vector3 PlayerPosition => player != null
                                   ? player.transform.position
                                   : transform.position;

    public Vector3 RoomSize => roomSize;

    private void Awake()
    {
        // Looked up only once, so if no PlayerHealth exists at Awake, every later threat
        // notification returns early.
        player = FindFirstObjectByType<PlayerHealth>();
    }

    public void NotifyGeneratorAttacked() => NotifyResidentThreat();

    public void NotifyResidentThreat()
    {
        if (player == null || player.IsDead)
            return;

        // This overwrites the expiry rather than extending it: at time 10 with the default 15,
        // alertUntil becomes 25 even if it was later before.
        alertUntil = Time.time + alarmDuration;
        if (guards != null)
            guards.AlertFromGenerator(PlayerPosition, alertUntil);
    }

    internal void ExtendAlarm(float expires)
    {
        // Max keeps the later expiry, so a smaller value never shortens the current alarm.
        alertUntil = Mathf.Max(alertUntil, expires);
    }

    public bool Contains(Vector3 point, float margin = 0.3f)
    {
        // Offsets are taken along the world axes, so any rotation of the zone is not applied.
        Vector3 local = point - transform.position;
        // With the defaults (24 wide, 12 deep, margin 0.3), a point passes only if |x| ≤ 11.7, |z|
        // ≤ 5.7 and y is between -0.8 and 8 relative to the transform.
        if (Mathf.Abs(local.x) > roomSize.x * 0.5f - margin ||
            Mathf.Abs(local.z) > roomSize.z * 0.5f - margin ||
            local.y < -0.8f || local.y > roomSize.y)
        {
            return false;
        }

        if (generator == null)
            return true;

        // Projecting onto the horizontal plane drops any height difference, so only the XZ
        // distance is compared with the radius.
        Vector3 offset = Vector3.ProjectOnPlane(
            point - generator.transform.position,
            Vector3.up);
        return offset.magnitude <= maximumDistanceFromGenerator;
    }

    public Vector3 ClampPosition(Vector3 point)
    {
        Vector3 center = transform.position;
        point.x = Mathf.Clamp(point.x,
                              center.x - roomSize.x * 0.5f + 0.8f,
                              center.x + roomSize.x * 0.5f - 0.8f);
        point.z = Mathf.Clamp(point.z,
                              center.z - roomSize.z * 0.5f + 0.8f,
                              center.z + roomSize.z * 0.5f - 0.8f);
        // The result is flattened to the zone's height.
        point.y = center.y;

        if (generator != null)
        {
            Vector3 offset = Vector3.ProjectOnPlane(
                point - generator.transform.position,
                Vector3.up);
            // The clamp radius is one metre inside the Contains radius. With the default 22,
            // allowed is 21, so a point 30 m away is moved along the line toward the generator
            // until it is 21 m away.
            float allowed = maximumDistanceFromGenerator - 1f;
            if (offset.magnitude > allowed)
            {
                point = generator.transform.position + offset.normalized * allowed;
                // The generator's height may differ from the zone's, so y is reset after the
                // radial pull.
                point.y = center.y;
            }
        }

        return point;
    }

    public bool AllowsPath(UnityEngine.AI.NavMeshPath path)
    {
        // Uses a tighter margin of 0.1. Only the corners are tested, not the segments between
        // them, and a path with no corners is accepted.
        foreach (Vector3 corner in path.corners)
        {
            if (!Contains(corner, 0.1f))
                return false;
        }
        return true;
    }

    private void OnDrawGizmosSelected()
    {
        // The cube is lifted by half the room height so that its bottom sits at the transform,
        // matching the vertical range in Contains apart from the -0.8 allowance.
        Gizmos.color = new Color(1f, 0.7f, 0.15f, 0.8f);
        Gizmos.DrawWireCube(transform.position + Vector3.up * roomSize.y * 0.5f,
                            roomSize);
    }
}
